using Bratano.Core.Data;
using Bratano.Core.Models;

namespace Bratano.Core.Engine;

public static partial class GameEngine
{
    /// <summary>
    /// Resolves a single NPC instance in the player's current location by matching the
    /// spoken name against its definition and its <see cref="NpcSpawnPoint"/> catalog row,
    /// whose overrides win over the definition's in <see cref="ResolveNpcDefinition"/>.
    /// When more than one candidate matches, a narrowing that leaves exactly one candidate
    /// wins; otherwise candidates with differing display names make the lookup ambiguous.
    /// </summary>
    private static (NpcLookupResult Result, NpcInstance? Instance, NpcDefinition? Definition, string? ResolvedName, IReadOnlyList<string>? MatchSetDisplayNames) ResolveNpc(
        WorldDbContext world,
        SaveDbContext save,
        PlayerState player,
        string npcName)
    {
        var instances = save.NpcInstances.Where(n => n.LocationId == player.CurrentLocationId).ToList();
        var defIds = instances.Select(n => n.NpcDefinitionId).Distinct().ToList();
        // Definitions are fetched once for all instances here, which avoids a query per instance
        // inside the matching loop.
        var defs = world.NpcDefinitions.Where(d => defIds.Contains(d.Id)).ToDictionary(d => d.Id);
        var spawnIds = instances.Where(n => n.SourceSpawnPointId != null).Select(n => n.SourceSpawnPointId!.Value).ToList();
        var spawns = world.NpcSpawnPoints.Where(spawn => spawnIds.Contains(spawn.Id)).ToDictionary(spawn => spawn.Id);
        // Every instance's definition must have loaded, because the indexer throws on a missing
        // id. An instance with no spawn point is looked up under -1.
        var matched = instances
            .Where(i => MatchesNpcName(defs[i.NpcDefinitionId], spawns.GetValueOrDefault(i.SourceSpawnPointId ?? -1), npcName))
            .ToList();

        // The narrowing is used only when it leaves exactly one candidate. If it leaves zero or
        // several, the full match set stays and goes on to the display-name check below.
        if (matched.Count > 1)
        {
            var jonahNarrowed = matched
                .Where(i => JonahHandAwareness.IsNamedJonah(defs[i.NpcDefinitionId]))
                .ToList();
            if (jonahNarrowed.Count == 1)
            {
                matched = jonahNarrowed;
            }
        }

        if (matched.Count == 0)
        {
            return (NpcLookupResult.NotFound, null, null, null, null);
        }

        // Names are compared case-insensitively, so several instances showing the same name count
        // as one name. They are not ambiguous, and the first one wins.
        var matchSetDisplayNames = matched.Select(i => ResolveNpcDefinition(defs[i.NpcDefinitionId], spawns.GetValueOrDefault(i.SourceSpawnPointId ?? -1)).Name).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        if (matched.Count > 1 && matchSetDisplayNames.Count > 1)
        {
            return (NpcLookupResult.Ambiguous, null, null, null, matchSetDisplayNames);
        }

        // From here on the match is either unique or every candidate shares one display name, so
        // taking the first is deterministic only as far as the query order is.
        var instance = matched[0];
        var baseDefinition = defs[instance.NpcDefinitionId];
        var mergedDefinition = ResolveNpcDefinition(baseDefinition, spawns.GetValueOrDefault(instance.SourceSpawnPointId ?? -1));
        return (NpcLookupResult.Found, instance, mergedDefinition, mergedDefinition.Name, null);
    }

    /// <summary>
    /// Resolves <paramref name="npcName"/> in <paramref name="player"/>'s current location
    /// and returns the resolved instance's id and display name, or the ambiguous candidates.
    /// </summary>
    public static (TalkResult Result, int? NpcInstanceId, string? ResolvedName, IReadOnlyList<string>? MatchSetDisplayNames) TryTalkTo(
        WorldDbContext world, SaveDbContext save, PlayerState player, string npcName)
    {
        var (npcResult, instance, _, resolvedName, matchSetDisplayNames) = ResolveNpc(world, save, player, npcName);
        return npcResult switch
        {
            NpcLookupResult.NotFound => (TalkResult.NpcNotFound, null, null, null),
            NpcLookupResult.Ambiguous => (TalkResult.Ambiguous, null, null, matchSetDisplayNames),
            _ => (TalkResult.Success, instance!.Id, resolvedName, null),
        };
    }

    /// <summary>
    /// Returns the greeting for an NPC instance, with its <see cref="NpcSpawnPoint"/>
    /// catalog row's override applied, or null when the instance is unknown or has none.
    /// </summary>
    public static string? GetNpcGreeting(WorldDbContext world, SaveDbContext save, int npcInstanceId)
    {
        // An unknown id yields null rather than throwing. A missing definition still throws at the
        // Single below.
        var instance = save.NpcInstances.SingleOrDefault(candidate => candidate.Id == npcInstanceId);
        if (instance is null)
        {
            return null;
        }

        var baseDefinition = world.NpcDefinitions.Single(candidate => candidate.Id == instance.NpcDefinitionId);
        var spawn = instance.SourceSpawnPointId is { } spawnId
            ? world.NpcSpawnPoints.SingleOrDefault(candidate => candidate.Id == spawnId)
            : null;
        var mergedDefinition = ResolveNpcDefinition(baseDefinition, spawn);
        return mergedDefinition.GreetingText;
    }

    /// <summary>
    /// Returns the goodbye line for an NPC instance, with its <see cref="NpcSpawnPoint"/>
    /// catalog row's override applied, or null when the instance is unknown or has none.
    /// </summary>
    public static string? GetNpcFarewell(WorldDbContext world, SaveDbContext save, int npcInstanceId)
    {
        var instance = save.NpcInstances.SingleOrDefault(candidate => candidate.Id == npcInstanceId);
        if (instance is null)
        {
            return null;
        }

        var baseDefinition = world.NpcDefinitions.Single(candidate => candidate.Id == instance.NpcDefinitionId);
        var spawn = instance.SourceSpawnPointId is { } spawnId
            ? world.NpcSpawnPoints.SingleOrDefault(candidate => candidate.Id == spawnId)
            : null;
        var mergedDefinition = ResolveNpcDefinition(baseDefinition, spawn);
        return mergedDefinition.FarewellText;
    }

    /// <summary>
    /// A confused line picked at random from <see cref="ConfusedResponseTemplates"/>;
    /// substitutes <paramref name="npcName"/> for any template that uses the placeholder.
    /// </summary>
    private static string PickConfusedResponse(string npcName) =>
        string.Format(ConfusedResponseTemplates[ConfusedResponseRandom.Next(ConfusedResponseTemplates.Length)], npcName);

    /// <summary>
    /// True when the save carries the named story flag.
    /// </summary>
    private static bool IsFlagSet(SaveDbContext save, string flagKey) =>
        save.StoryFlags.Any(f => f.Key == flagKey);

    /// <summary>
    /// Idempotently sets <paramref name="flagKey"/>, saving only when a write actually happens.
    /// </summary>
    private static void SetFlag(SaveDbContext save, string flagKey)
    {
        // The existence check makes repeated topics harmless. No duplicate flag row is added and
        // no save happens.
        if (IsFlagSet(save, flagKey))
        {
            return;
        }

        save.StoryFlags.Add(new StoryFlag { Key = flagKey });
        // This SaveChanges also flushes any other pending changes on the save context.
        save.SaveChanges();
    }

    /// <summary>
    /// Resolves <paramref name="npcName"/> against the player's current location, or falls
    /// back to the currently addressed NPC (or the only NPC present), then matches the
    /// definition's <see cref="NpcDialogueTopic"/> rows against <paramref name="topic"/>:
    /// the pending follow-up topic first, then the remaining topics. A matched topic sets its
    /// flag and runs its story events; otherwise an introduction question gets the
    /// introduction, and anything else the default or a confused response. Both the CLI
    /// shell and the desktop surface go through here so the behaviour is identical in both.
    /// </summary>
    public static (SayResult Result, string? ResolvedName, string? ResponseText, int? ResolvedNpcInstanceId, IReadOnlyList<string>? MatchSetDisplayNames) TrySayToNpc(
        WorldDbContext world,
        SaveDbContext save,
        PlayerState player,
        string? topic,
        string? npcName,
        int? currentlyAddressedNpcInstanceId)
    {
        NpcInstance npcInstance;
        NpcDefinition npcDefinition;
        if (npcName is not null)
        {
            var (npcResult, resolvedInstance, mergedDefinition, _, matchSetDisplayNames) = ResolveNpc(world, save, player, npcName);
            switch (npcResult)
            {
                case NpcLookupResult.NotFound:
                    return (SayResult.NpcNotFound, null, null, null, null);
                case NpcLookupResult.Ambiguous:
                    return (SayResult.Ambiguous, null, null, null, matchSetDisplayNames);
            }

            npcInstance = resolvedInstance!;
            npcDefinition = mergedDefinition!;
        }
        else
        {
            // A null instance leads into the fallback below. An addressed NPC who has left the
            // location is treated the same as no one being addressed.
            npcInstance = currentlyAddressedNpcInstanceId is null
                ? null!
                : save.NpcInstances.SingleOrDefault(n => n.Id == currentlyAddressedNpcInstanceId && n.LocationId == player.CurrentLocationId)!;
            if (npcInstance is null)
            {
                var candidates = save.NpcInstances.Where(n => n.LocationId == player.CurrentLocationId).ToList();
                // With exactly one NPC present, the player can speak without naming anyone. With
                // two or more, someone has to be named first.
                if (candidates.Count == 1)
                {
                    npcInstance = candidates[0];
                }
                else
                {
                    return candidates.Count == 0
                        ? (SayResult.NoOneHere, null, null, null, null)
                        : (SayResult.NoOneAddressed, null, null, null, null);
                }
            }

            // The spawn point's catalog row overrides win over the definition.
            var npcDefinitionBase = world.NpcDefinitions.Single(d => d.Id == npcInstance.NpcDefinitionId);
            NpcSpawnPoint? spawn = null;
            if (npcInstance.SourceSpawnPointId is { } spawnIdForOverride)
            {
                spawn = world.NpcSpawnPoints.SingleOrDefault(candidate => candidate.Id == spawnIdForOverride);
            }
            npcDefinition = ResolveNpcDefinition(npcDefinitionBase, spawn);
        }

        var definitionTopics = world.NpcDialogueTopics
            .Where(t => t.NpcDefinitionId == npcDefinition.Id).ToList();

        var sourceSpawnId = npcInstance.SourceSpawnPointId;
        // A spawn point's prefix keeps the flags of the same definition at different spawns apart.
        // For example, prefix "inn_" and flag "metGuard" give "inn_metGuard".
        var storyFlagPrefix = sourceSpawnId is { } spawnId
            ? world.NpcSpawnPoints.Where(spawn => spawn.Id == spawnId).Select(spawn => spawn.StoryFlagPrefix).SingleOrDefault()
            : null;

        string ResolveFlagKey(string flagKey) =>
            storyFlagPrefix is null ? flagKey : storyFlagPrefix + flagKey;

        // A topic gated by a flag is open only once that flag is set.
        bool IsTopicOpen(NpcDialogueTopic t) =>
            string.IsNullOrWhiteSpace(t.RequiresFlag) || IsFlagSet(save, ResolveFlagKey(t.RequiresFlag));

        NpcDialogueTopic? matchedTopic = null;

        // Pending-follow-up bind, applied before keyword matching: the topic the player
        // was just offered is matched first.
        if (npcInstance.PendingFollowUpTopicId is { } pendingTopicId)
        {
            // The pending topic's follow-ups are matched first, so their keywords win over an
            // equal or longer trigger on another topic.
            matchedTopic = MatchDialogueTopic(definitionTopics.Where(t => t.ParentTopicId == pendingTopicId && IsTopicOpen(t)), topic);
        }

        if (matchedTopic is null)
        {
            matchedTopic = MatchDialogueTopic(definitionTopics.Where(t => t.ParentTopicId == null && IsTopicOpen(t)), topic);
        }

        string responseText;
        if (matchedTopic is not null)
        {
            if (matchedTopic.SetsFlag is { } newFlag)
            {
                SetFlag(save, ResolveFlagKey(newFlag));
            }

            var hasFollowUpTopics = definitionTopics.Any(t => t.ParentTopicId == matchedTopic.Id);
            // The matched topic becomes the pending follow-up only when it has follow-up topics.
            // Otherwise any earlier follow-up is cleared.
            npcInstance.PendingFollowUpTopicId = hasFollowUpTopics
                ? matchedTopic.Id
                : null;

            // The turn count is read before the increment at the end, so the first exchange uses
            // variant 0.
            responseText = SelectAuthoredResponse(matchedTopic.ResponseText, npcInstance.DialogueTurnCount);
            // Story events run after the flag is set, so events can see it. Their text comes after
            // the reply, separated by blank lines.
            var events = RunStoryEvents(world, save, player, "CompleteDialogue", matchedTopic.Id);

            if (events.Count > 0)
            {
                responseText += "\n\n" + string.Join("\n\n", events);
            }
        }
        else if (IsBasicNpcIntroductionQuestion(topic))
        {
            responseText = BuildNpcIntroductionResponse(npcDefinition, npcInstance.DialogueTurnCount);
            npcInstance.PendingFollowUpTopicId = null;
        }
        else
        {
            responseText = string.IsNullOrWhiteSpace(npcDefinition.DefaultResponseText)
                ? PickConfusedResponse(npcDefinition.Name)
                : SelectAuthoredResponse(npcDefinition.DefaultResponseText, npcInstance.DialogueTurnCount);
        }

        // Every successful branch advances the turn count and saves. This also persists the
        // PendingFollowUpTopicId changes made above.
        npcInstance.DialogueTurnCount++;
        save.SaveChanges();
        return (SayResult.Success, npcDefinition.Name, responseText, npcInstance.Id, null);
    }

    /// <summary>
    /// True when the player's text is a plain greeting or a question about who the NPC is.
    /// </summary>
    internal static bool IsBasicNpcIntroductionQuestion(string? playerText) =>
        NormalizeDialoguePhrase(playerText) is
            "hello" or "hi" or "greetings" or "good morning" or "good afternoon" or "good evening"
            or "who are you" or "who are you then" or "who am i talking to" or "identify yourself"
            or "introduce yourself" or "tell me about yourself" or "tell me your name"
            or "name" or "your name" or "what is your name" or "what's your name" or "whats your name"
            or "what is your role" or "what's your role" or "whats your role"
            or "what is your job" or "what's your job" or "whats your job"
            or "what do you do" or "what do you know" or "what can i ask you" or "how can you help"
            or "why are you here" or "what are you doing here"
            or "where are you from" or "where do you come from";

    /// <summary>
    /// The NPC's greeting when it has one; otherwise a self-introduction by name,
    /// followed by the description when there is one.
    /// </summary>
    internal static string BuildNpcIntroductionResponse(NpcDefinition npc, int turnCount)
    {
        if (!string.IsNullOrWhiteSpace(npc.GreetingText))
        {
            return SelectAuthoredResponse(npc.GreetingText, turnCount);
        }

        if (!string.IsNullOrWhiteSpace(npc.Description))
        {
            // The description is trimmed so stray whitespace does not end up inside the sentence.
            return $"{npc.Name} answers, \"I am {npc.Name}.\" {npc.Description.Trim()}";
        }

        return $"{npc.Name} answers, \"I am {npc.Name}.\"";
    }

    /// <summary>
    /// Copies the definition with the <see cref="NpcSpawnPoint"/> catalog row's name,
    /// description, greeting, default and farewell overrides applied; a missing spawn
    /// point or a null override keeps the definition's own text.
    /// </summary>
    private static NpcDefinition ResolveNpcDefinition(NpcDefinition definition, NpcSpawnPoint? spawn)
    {
        // A fresh object is built, so applying overrides never writes to the loaded definition.
        // Aliases and the portrait always come from the definition.
        return new NpcDefinition
        {
            Id = definition.Id,
            DefinitionKey = definition.DefinitionKey,
            Aliases = definition.Aliases,
            Name = spawn?.NameOverride ?? definition.Name,
            Description = spawn?.DescriptionOverride ?? definition.Description,
            GreetingText = spawn?.GreetingTextOverride ?? definition.GreetingText,
            DefaultResponseText = spawn?.DefaultResponseTextOverride ?? definition.DefaultResponseText,
            FarewellText = spawn?.FarewellTextOverride ?? definition.FarewellText,
            DialoguePortraitPath = definition.DialoguePortraitPath
        };
    }

    private static NpcDialogueTopic? MatchDialogueTopic(IEnumerable<NpcDialogueTopic> topics, string? playerText)
    {
        var normalizedText = NormalizeDialoguePhrase(playerText);
        // Padding both sides lets a trigger match only whole words. For example, "hi" matches "oh
        // hi there" but not "this".
        var paddedText = " " + normalizedText + " ";

        // Keyword may hold ';'-separated variants of one topic; the longest matching
        // trigger wins, then the lowest topic id.
        return topics
            .SelectMany(topic => SplitTriggerPhrases(topic.Keyword).Select(trigger => new { Topic = topic, Trigger = NormalizeDialoguePhrase(trigger) }))
            .Where(candidate => candidate.Trigger.Length > 0)
            .Where(candidate => paddedText.Contains(" " + candidate.Trigger + " ", StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(candidate => candidate.Trigger.Length)
            .ThenBy(candidate => candidate.Topic.Id)
            .Select(candidate => candidate.Topic)
            .FirstOrDefault();
    }

    private static IEnumerable<string> SplitTriggerPhrases(string value) =>
        value.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

    private static string NormalizeDialoguePhrase(string value)
    {
        // Typographic apostrophes are folded to ASCII so that "what’s" and "what's" normalize
        // alike. Any run of characters other than letters, digits and apostrophes becomes one
        // space. For example, "Who are you?!" becomes "who are you".
        var normalized = (value ?? string.Empty).ToLowerInvariant().Replace('’', '\'');
        normalized = System.Text.RegularExpressions.Regex.Replace(normalized, @"[^\p{L}\p{N}']+", " ");
        return normalized.Trim();
    }

    private static string SelectAuthoredResponse(string authoredText, int turnCount)
    {
        // Variants are separated by a line holding only "---", with optional surrounding
        // whitespace. A "---" inside a line does not split.
        var responses = System.Text.RegularExpressions.Regex
            .Split(authoredText.Trim(), @"(?:\r?\n)\s*---\s*(?:\r?\n)")
            .Select(response => response.Trim())
            .Where(response => response.Length > 0)
            .ToArray();

        // This is reached only when every piece trimmed to empty. The trimmed input is then
        // returned as is.
        if (responses.Length == 0)
        {
            return authoredText.Trim();
        }

        // Variants rotate by turn. With 3 variants, turn 4 gives index 1. Math.Abs keeps a
        // negative count inside the array bounds.
        var index = Math.Abs(turnCount % responses.Length);
        return responses[index];
    }

    /// <summary>
    /// Releases <paramref name="currentlyAddressedNpcInstanceId"/> when that NPC is still at
    /// the player's current <see cref="PlayerState.CurrentLocationId"/>, clearing its pending
    /// follow-up. Fails (<see cref="EndConversationResult.NoOneAddressed"/>) when no one is
    /// addressed or the addressed NPC is not here.
    /// </summary>
    public static (EndConversationResult Result, string? NpcName) TryEndConversation(WorldDbContext world, SaveDbContext save, PlayerState player, int? currentlyAddressedNpcInstanceId)
    {
        if (currentlyAddressedNpcInstanceId is null)
        {
            return (EndConversationResult.NoOneAddressed, null);
        }

        var npcInstance = save.NpcInstances.SingleOrDefault(n => n.Id == currentlyAddressedNpcInstanceId && n.LocationId == player.CurrentLocationId);

        if (npcInstance is null)
        {
            return (EndConversationResult.NoOneAddressed, null);
        }

        // The follow-up is cleared so the next conversation with this NPC starts from keyword
        // matching rather than the old pending topic.
        npcInstance.PendingFollowUpTopicId = null;
        save.SaveChanges();
        // The name comes from the base definition, with no spawn-point name override applied.
        var npcDefinition = world.NpcDefinitions.Single(d => d.Id == npcInstance.NpcDefinitionId);
        return (EndConversationResult.Success, npcDefinition.Name);
    }
}
