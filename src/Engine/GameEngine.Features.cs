/*
 * Handles player commands aimed at fixed scenery in the current location (examining, reading,
 * talking to and manipulating features), plus examining NPCs. Each feature handler loads the
 * location's features, filters them by name and aliases, narrows them with
 * DisambiguateFeaturesByExactName, and reports Ambiguous with the distinct nouns when more than
 * one noun remains. Examining and manipulating call ApplyFeatureDiscoveries against the save. A
 * manipulation sets a per-feature flag, so repeating it gives a fixed reply.
 * ResolveFeatureExamineText supplies fallback text and adds door state for features that reveal a
 * discovered door exit.
 */
using Microsoft.EntityFrameworkCore;
using Bratano.Core.Data;
using Bratano.Core.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Bratano.Core.Engine;

public static partial class GameEngine
{
    /// <summary>
    /// Converts the NPC lookup into an examine result. The default branch covers every result other
    /// than NotFound and Ambiguous and relies on the name and definition being set. Discovery
    /// messages are always null here.
    /// </summary>
    private static (ExamineResult Result, string? NpcName, string? Description, IReadOnlyList<string>? NoundMatches, IReadOnlyList<string>? DiscoveryMessages) TryExamineNpc(
        WorldDbContext world, SaveDbContext save, PlayerState player, string npcName)
    {
        var (result, _, definition, resolvedName, noundMatches) = ResolveNpc(world, save, player, npcName);
        switch (result)
        {
            case NpcLookupResult.NotFound:
                return (ExamineResult.ItemNotFound, null, null, null, null);
            case NpcLookupResult.Ambiguous:
                return (ExamineResult.Ambiguous, null, null, noundMatches, null);
            default:
                return (ExamineResult.Success, resolvedName!, definition!.Description, null, null);
        }
    }

    private static (ExamineResult Result, string? ResolvedName, string? Description, IReadOnlyList<string>? NoundMatches, IReadOnlyList<string>? DiscoveryMessages) TryExamineLocationFeature(
        WorldDbContext world, SaveDbContext save, PlayerState player, string itemName, bool allowTypoMatch)
    {
        // Only the location filter runs in the database; ToList pulls the rows into memory so that
        // the C# MatchesName method can be applied to each one.
        var matches = world.LocationFeatures
            .Where(f => f.LocationId == player.CurrentLocationId)
            .ToList()
            .Where(f => MatchesName(f.Noun, itemName, f.Aliases, allowTypoMatch))
            .ToList();
        matches = DisambiguateFeaturesByExactName(matches, itemName);

        if (matches.Count == 0)
            return (ExamineResult.ItemNotFound, null, null, null, null);

        // Several matches that share one noun, compared case-insensitively, are not ambiguous. For
        // example, "Door" and "door" collapse to one noun, so matches[0] is used.
        if (matches.Count > 1)
        {
            var nouns = matches.Select(f => f.Noun).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            if (nouns.Count > 1)
                return (ExamineResult.Ambiguous, null, null, nouns, null);
        }

        var feature = matches[0];
        // Discoveries come only from features that accept the "examine" verb, but the
        // ExamineFeature story events run either way. An empty discovery list is returned as null.
        var discoveries = FeatureUsesVerb(feature, "examine")
            ? ApplyFeatureDiscoveries(world, save, player, feature)
            : [];
        discoveries.AddRange(RunStoryEvents(world, save, player, "ExamineFeature", feature.Id));
        return (ExamineResult.Success, feature.Noun, ResolveFeatureExamineText(world, save, feature), null, discoveries.Count == 0 ? null : discoveries);
    }

    /// <summary>
    /// Reports whether the target's words appear as a consecutive whole-word run in the location
    /// description, ignoring case.
    /// </summary>
    private static bool LocationDescriptionContainsTarget(WorldDbContext world, int locationId, string target)
    {
        var description = world.Locations
            .Where(location => location.Id == locationId)
            .Select(location => location.Description)
            .SingleOrDefault();
        if (string.IsNullOrWhiteSpace(description)) return false;

        // Hyphens and underscores count as spaces, and a word is a run of letters, digits or
        // apostrophes. For example, "oak-tree" becomes [oak, tree], which matches starting at word
        // 2 of "An old oak tree stands".
        var visibleWords = Regex.Matches(description.Replace('-', ' ').Replace('_', ' '), @"[\p{L}\p{N}']+")
            .Select(match => match.Value).ToArray();
        var targetWords = Regex.Matches(target.Replace('-', ' ').Replace('_', ' '), @"[\p{L}\p{N}']+")
            .Select(match => match.Value).ToArray();
        // A target with no words never matches. If the target has more words than the description,
        // the loop body never runs and the result is false.
        if (targetWords.Length == 0) return false;
        for (var start = 0; start <= visibleWords.Length - targetWords.Length; start++)
            if (targetWords.Select((word, offset) => word.Equals(visibleWords[start + offset], StringComparison.OrdinalIgnoreCase)).All(matches => matches))
                return true;
        return false;
    }

    /// <summary>
    /// Only features with non-empty OtherActionText can be talked to, and that text is the reply.
    /// MatchesName is called without the typo flag here.
    /// </summary>
    public static (ExamineResult Result, string? Text, IReadOnlyList<string>? NoundMatches) TryTalkToVisibleFeature(
        WorldDbContext world, PlayerState player, string target)
    {
        var matches = world.LocationFeatures
            .Where(feature => feature.LocationId == player.CurrentLocationId && feature.OtherActionText != "")
            .ToList()
            .Where(feature => MatchesName(feature.Noun, target, feature.Aliases))
            .ToList();
        matches = DisambiguateFeaturesByExactName(matches, target);
        if (matches.Count == 0) return (ExamineResult.ItemNotFound, null, null);

        var nouns = matches.Select(feature => feature.Noun).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        if (nouns.Count > 1) return (ExamineResult.Ambiguous, null, nouns);
        return (ExamineResult.Success, matches[0].OtherActionText, null);
    }

    /// <summary>
    /// Uses the feature's own text first. Otherwise it picks a random non-empty examine response
    /// for the location, and if there are none it uses a fixed sentence.
    /// </summary>
    private static string ResolveFeatureExamineText(WorldDbContext world, SaveDbContext save, LocationFeature feature)
    {
        var text = feature.Text;
        if (string.IsNullOrWhiteSpace(text))
        {
            var alternatives = world.LocationExamineResponses
                .Where(response => response.LocationId == feature.LocationId && response.Text != "")
                .Select(response => response.Text)
                .ToList();
            text = alternatives.Count == 0
                ? "You look more closely, but find nothing else of note."
                : alternatives[System.Random.Shared.Next(alternatives.Count)];
        }
        // Door state is appended only when the revealed exit has a door, the exit is discovered,
        // and the feature's name matches the door's display noun (default "door").
        if (feature.RevealsExitId is not { } exitId) return text;
        var exit = world.Exits.SingleOrDefault(candidate => candidate.Id == exitId && candidate.DoorId != null);
        if (exit == null || !IsExitDiscovered(save, exit)) return text;

        var door = world.Doors.Single(candidate => candidate.Id == exit.DoorId);
        var noun = string.IsNullOrWhiteSpace(door.DisplayNoun) ? "door" : door.DisplayNoun.Trim();
        if (!MatchesName(feature.Noun, noun, feature.Aliases)) return text;
        // Open is checked before locked, so an open door is never reported as locked. The result
        // reads, for example, "The gate is closed and locked."
        var state = IsDoorOpen(save, door.Id, door.StartsOpen)
            ? "open"
            : IsDoorLocked(world, save, door.Id, door.StartsLocked)
                ? "closed and locked"
                : "closed";
        return $"{text.TrimEnd()} The {noun} is {state}.";
    }

    /// <summary>
    /// NotReadable is returned when something matches but none of the matches accept "read". The
    /// first match's noun is returned so the reply can name it. Ambiguity is judged only among the
    /// readable matches.
    /// </summary>
    public static (ReadResult Result, string? ResolvedNoun, string? Text, IReadOnlyList<string>? NoundMatches) TryReadFeature(
        WorldDbContext world, PlayerState player, string noun)
    {
        var matches = world.LocationFeatures
            .Where(feature => feature.LocationId == player.CurrentLocationId)
            .ToList()
            .Where(feature => MatchesName(feature.Noun, noun, feature.Aliases))
            .ToList();
        matches = DisambiguateFeaturesByExactName(matches, noun);
        if (matches.Count == 0) return (ReadResult.ItemNotFound, null, null, null);

        var readable = matches.Where(feature => FeatureUsesVerb(feature, "read")).ToList();
        if (readable.Count == 0) return (ReadResult.NotReadable, matches[0].Noun, null, null);
        var nouns = readable.Select(feature => feature.Noun).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        return nouns.Count > 1
            ? (ReadResult.Ambiguous, null, null, nouns)
            : (ReadResult.Success, readable[0].Noun, readable[0].Text, null);
    }

    /// <summary>
    /// A successful result may come from a door operation, a first-time action or a repeated
    /// action. Otherwise the result reports a missing match, an ambiguity, no effect, or a tool
    /// problem.
    /// </summary>
    public static (ManipulateResult Result, string? Text, IReadOnlyList<string>? NoundMatches, IReadOnlyList<string>? DiscoveryMessages) TryManipulateFeature(
        WorldDbContext world, SaveDbContext save, PlayerState player, string noun, string verb, string? namedTool = null, bool allowTypoMatch = true)
    {
        var matches = world.LocationFeatures
            .Where(feature => feature.LocationId == player.CurrentLocationId)
            .ToList()
            .Where(feature => MatchesName(feature.Noun, noun, feature.Aliases, allowTypoMatch))
            .ToList();
        matches = DisambiguateFeaturesByExactName(matches, noun);
        if (matches.Count == 0) return (ManipulateResult.NotFound, null, null, null);

        // With exactly one match, "pull" tries to open a door tied to the feature and "push" tries
        // to close it. If TryOperateFeatureDoor returns false, control falls through to the
        // verb-based handling below.
        if (matches.Count == 1 &&
            verb.Equals("pull", StringComparison.OrdinalIgnoreCase) &&
            TryOperateFeatureDoor(world, save, player, matches[0], open: true, out var pullMessage))
        {
            return (ManipulateResult.Success, pullMessage, null, null);
        }
        if (matches.Count == 1 &&
            verb.Equals("push", StringComparison.OrdinalIgnoreCase) &&
            TryOperateFeatureDoor(world, save, player, matches[0], open: false, out var pushMessage))
        {
            return (ManipulateResult.Success, pushMessage, null, null);
        }

        // When no match accepts the verb, ambiguity is judged over all matches. A single noun gets
        // its OtherActionText or the generic no-effect text.
        var actions = matches.Where(feature => FeatureUsesVerb(feature, verb)).ToList();
        if (actions.Count == 0)
        {
            var visibleNouns = matches.Select(feature => feature.Noun).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            if (visibleNouns.Count > 1) return (ManipulateResult.Ambiguous, null, visibleNouns, null);

            var visibleFeature = matches[0];
            var noEffectText = string.IsNullOrWhiteSpace(visibleFeature.OtherActionText)
                ? ResolveGenericNoEffectText(visibleFeature, verb)
                : visibleFeature.OtherActionText;
            return (ManipulateResult.NoEffect, noEffectText, null, null);
        }

        var actionNouns = actions.Select(feature => feature.Noun).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        if (actionNouns.Count > 1) return (ManipulateResult.Ambiguous, null, actionNouns, null);

        var feature = actions[0];
        // The tool checks run in order: an unknown tool definition gives MissingTool with the
        // feature's text, a named tool that doesn't match gives WrongTool, and only after that is
        // the inventory checked.
        if (feature.RequiredToolItemDefinitionId is { } requiredToolId)
        {
            var requiredTool = world.ItemDefinitions.SingleOrDefault(item => item.Id == requiredToolId);
            if (requiredTool == null)
                return (ManipulateResult.MissingTool, feature.MissingToolText, null, null);

            if (!string.IsNullOrWhiteSpace(namedTool) && !MatchesName(requiredTool.Name, namedTool, requiredTool.Aliases))
                return (ManipulateResult.WrongTool, null, null, null);

            // Any inventory instance of the required definition is enough, and nothing here
            // removes it.
            var hasTool = save.ItemInstances.Any(instance => instance.IsInInventory && instance.ItemDefinitionId == requiredToolId);
            if (!hasTool)
            {
                var text = string.IsNullOrWhiteSpace(feature.MissingToolText)
                    ? "You need a " + requiredTool.Name + " to do that."
                    : feature.MissingToolText;
                return (ManipulateResult.MissingTool, text, null, null);
            }
        }

        // The flag key includes the feature id. On a repeat, discoveries are still applied again,
        // but the reply is a fixed "already been dealt with" sentence.
        var actionFlag = $"feature-action-{feature.Id}";
        if (IsFlagSet(save, actionFlag))
        {
            var repeatedDiscoveries = ApplyFeatureDiscoveries(world, save, player, feature);
            return (ManipulateResult.Success, $"The {feature.Noun} has already been dealt with.", null, repeatedDiscoveries.Count == 0 ? null : repeatedDiscoveries);
        }

        // Discoveries are applied before the flag is set. When RevealText is empty, the examine
        // text, including any door state, is used instead.
        var discoveryMessages = ApplyFeatureDiscoveries(world, save, player, feature);
        SetFlag(save, actionFlag);
        var revealText = string.IsNullOrWhiteSpace(feature.RevealText)
            ? ResolveFeatureExamineText(world, save, feature)
            : feature.RevealText;
        return (ManipulateResult.Success, revealText, null, discoveryMessages.Count == 0 ? null : discoveryMessages);
    }
}
