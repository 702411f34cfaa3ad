/*
 * Turns game state into player-facing text and resolves asset paths for the session. Item groups,
 * contents lists and speech lines are built by small static helpers that pick articles, counts and
 * connecting words. Location images, NPC and creature portraits and audio files are resolved
 * against the world path, with audio falling back through the chain of parent areas. Arrival
 * triggers and story events are run, and their messages are written out. The file also declares
 * selector tables and small records for the class.
 */
using Microsoft.EntityFrameworkCore;
using Bratano.Core.Data;
using Bratano.Core.Engine;
using Bratano.Core.Models;
using Bratano.Core.Parsing;

namespace Bratano.Core.Session;

public partial class GameSession : IDisposable
{
    private static string IndefiniteArticle(string noun)
    {
        // An empty or all-space noun yields '\0', which is not a vowel, so it gets "a". "apple"
        // gives "an".
        var firstCharacter = noun.TrimStart().FirstOrDefault();
        return "aeiou".Contains(char.ToLowerInvariant(firstCharacter)) ? "an" : "a";
    }

    private static string FormatPlacedObjectGroup(
        IEnumerable<ItemInstance> instances,
        ItemDefinition definition,
        IReadOnlyDictionary<int, SpawnPoint> sourceSpawns)
    {
        var group = instances.ToList();
        // For items with a gold value, each instance counts as its source spawn's Quantity, with a
        // floor of 1. An instance whose spawn is missing counts as 1. Spawns with quantities 5 and
        // 0 give 5 + 1 = 6. Other items count instances.
        var visibleCount = definition.GoldValue > 0
            ? group.Sum(instance =>
                instance.SourceSpawnPointId is { } spawnId && sourceSpawns.TryGetValue(spawnId, out var spawn)
                    ? Math.Max(1, spawn.Quantity)
                    : 1)
            : group.Count;
        if (visibleCount > 1)
        {
            // Items without gold value get "×", as in "3 × Torch". Items with gold value get a
            // plain count, as in "6 Coins".
            return definition.GoldValue <= 0
                ? $"{visibleCount} × {definition.Name}"
                : $"{visibleCount} {definition.Name}";
        }

        // A single item without gold value gets an article ("a lantern"). A single gold item shows
        // its bare name.
        return definition.GoldValue <= 0
            ? $"{IndefiniteArticle(definition.Name)} {definition.Name}"
            : definition.Name;
    }

    /// <summary>
    /// No serial comma is used: three names give "a, b and c". An empty list gives "nothing".
    /// </summary>
    private static string FormatContentsList(IReadOnlyList<string> names) =>
        names.Count switch
        {
            0 => "nothing",
            1 => names[0],
            2 => $"{names[0]} and {names[1]}",
            _ => string.Join(", ", names.Take(names.Count - 1)) + $" and {names[^1]}"
        };

    internal static List<string> FormatContainedItemNames(IEnumerable<ItemDefinition> items) =>
        CollapseRepeatedDisplayNames(items.Select(item => item.Name));

    /// <summary>
    /// Grouping ignores case, so "Key", "key" and "Lamp" become "2 × Key" and "Lamp". The first
    /// spelling seen is the one kept, and groups stay in first-appearance order.
    /// </summary>
    internal static List<string> CollapseRepeatedDisplayNames(IEnumerable<string> names) =>
        names.GroupBy(name => name, StringComparer.OrdinalIgnoreCase)
            .Select(group => $"{(group.Count() == 1 ? group.Key : $"{group.Count()} × {group.Key}")}")
            .ToList();

    private static string DescribePlayerSpeech(ParsedCommand command, string npcName)
    {
        // A null noun becomes empty text, so every branch still builds a sentence.
        var spoken = command.Noun ?? "";
        var addressee = FormatNpcReference(npcName);
        return command.DialogueAct switch
        {
            DialogueAct.Ask when StartsWithQuestionWord(spoken) => $"You ask {addressee} {spoken}.",
            DialogueAct.Ask => $"You ask {addressee} about {spoken}.",
            DialogueAct.Tell when spoken.StartsWith("that ", StringComparison.OrdinalIgnoreCase) => $"You tell {addressee} {spoken}.",
            DialogueAct.Tell => $"You tell {addressee} about {spoken}.",
            _ => $"You say, \"{spoken}\", to {addressee}."
        };
    }

    private static string FormatNpcReference(string npcName)
    {
        // Names that already start with an article are returned unchanged, so no second article is
        // added.
        if (npcName.StartsWith("the ", StringComparison.OrdinalIgnoreCase) ||
            npcName.StartsWith("a ", StringComparison.OrdinalIgnoreCase) ||
            npcName.StartsWith("an ", StringComparison.OrdinalIgnoreCase))
        {
            return npcName;
        }

        var finalWord = npcName.Split(' ', StringSplitOptions.RemoveEmptyEntries).LastOrDefault();
        var descriptors = new[] { "figure", "traveller", "traveler", "stranger", "guard", "merchant",
            "innkeeper", "blacksmith", "villager", "priest", "soldier", "child", "woman", "man" };
        // "the" is added only when the last word is a generic descriptor. "hooded figure" becomes
        // "the hooded figure", while a proper name stays bare.
        return finalWord is not null && descriptors.Contains(finalWord, StringComparer.OrdinalIgnoreCase)
            ? $"the {npcName}"
            : npcName;
    }

    private static bool StartsWithQuestionWord(string topic)
    {
        var first = topic.Split(' ', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault();
        // The match is exact and case-sensitive, so "Why" is not counted. An empty topic gives
        // null and returns false.
        return first is "why" or "who" or "how" or "what" or "when" or "where" or "whether" or "if";
    }

    private static string Capitalize(string value) =>
        string.IsNullOrEmpty(value) ? value : char.ToUpperInvariant(value[0]) + value[1..];

    private string? ResolveImagePath(Location location)
    {
        var variant = GameEngine.GetDynamicLocationVariant(_world, _save, location.Id);
        // A non-blank image on the dynamic variant replaces the location's own image. A null path
        // returns null and is not resolved.
        var imagePath = string.IsNullOrWhiteSpace(variant?.ImagePath) ? location.ImagePath : variant.ImagePath;
        return imagePath is null
            ? null
            : AdventureAssetPaths.Resolve(_worldPath, AdventureAssetKind.Location, imagePath);
    }

    private void ApplyAndAnnounceArrivalTrigger()
    {
        // The arrival trigger is applied before the "EnterLocation" story events run, so its text
        // and damage print first.
        var result = GameEngine.ApplyArrivalTrigger(_world, _save, _player);
        var eventMessages = GameEngine.RunStoryEvents(_world, _save, _player, "EnterLocation", _player.CurrentLocationId);
        if (result is not null)
        {
            if (!string.IsNullOrWhiteSpace(result.Text)) _writeLine(result.Text);
            if (result.Damage > 0) _writeLine($"You lose {result.Damage} health.");
        }

        foreach (var eventMessage in eventMessages)
        {
            _writeLine(eventMessage);
        }

        // The blank separator line is written when a trigger result exists or any event produced a
        // message. This holds even if the result had no text and no damage.
        if (result is not null || eventMessages.Count > 0) _writeLine("");
    }

    private string? ResolvePortraitPath(string? portraitPath) =>
        string.IsNullOrWhiteSpace(portraitPath)
            ? null
            : AdventureAssetPaths.Resolve(_worldPath, AdventureAssetKind.NpcPortrait, portraitPath);

    private string? ResolveCreaturePortraitPath(string? portraitPath) =>
        string.IsNullOrWhiteSpace(portraitPath)
            ? null
            : AdventureAssetPaths.Resolve(_worldPath, AdventureAssetKind.CreaturePortrait, portraitPath);

    private (AudioLayerViewState? Ambience, AudioLayerViewState? Music) ResolveAudio(Location location)
    {
        // Areas are loaded untracked into a dictionary on each call, so the parent walk makes no
        // further queries.
        var areas = _world.Areas.AsNoTracking().ToDictionary(area => area.Id);
        var ambiencePath = location.AmbiencePath;
        var ambienceVolume = location.AmbienceVolume;
        var ambienceRepeat = location.AmbienceRepeat;
        var musicPath = location.MusicPath;
        var musicVolume = location.MusicVolume;
        var musicRepeat = location.MusicRepeat;
        // The location's own settings win. Each missing layer takes its path, volume and repeat
        // together from the nearest ancestor area that has a path.
        int? areaId = location.AreaId;
        var visited = new HashSet<int>();
        // The visited set ends the walk if the parent links form a cycle. A missing area id also
        // ends it.
        while (areaId.HasValue &&
               visited.Add(areaId.Value) &&
               areas.TryGetValue(areaId.Value, out var area))
        {
            if (string.IsNullOrWhiteSpace(ambiencePath) && !string.IsNullOrWhiteSpace(area.AmbiencePath))
            {
                ambiencePath = area.AmbiencePath;
                ambienceVolume = area.AmbienceVolume;
                ambienceRepeat = area.AmbienceRepeat;
            }

            if (string.IsNullOrWhiteSpace(musicPath) && !string.IsNullOrWhiteSpace(area.MusicPath))
            {
                musicPath = area.MusicPath;
                musicVolume = area.MusicVolume;
                musicRepeat = area.MusicRepeat;
            }
            // The walk stops once both layers have paths, because higher areas can no longer
            // change the result.
            if (!string.IsNullOrWhiteSpace(ambiencePath) && !string.IsNullOrWhiteSpace(musicPath)) break;
            areaId = area.ParentAreaId;
        }

        return (MakeAudioLayer(ambiencePath, ambienceVolume, ambienceRepeat, AdventureAssetKind.AmbienceAudio),
                MakeAudioLayer(musicPath, musicVolume, musicRepeat, AdventureAssetKind.MusicAudio));
    }

    private AudioLayerViewState? MakeAudioLayer(string? path, double volume, bool repeat, AdventureAssetKind kind)
    {
        if (string.IsNullOrWhiteSpace(path)) return null;
        var resolvedPath = AdventureAssetPaths.Resolve(_worldPath, kind, path);
        // A blank path gives no layer. Volume is clamped to the range 0 to 1, so 1.4 becomes 1 and
        // -0.2 becomes 0.
        return new AudioLayerViewState(resolvedPath, Math.Clamp(volume, 0, 1), repeat);
    }
    /// <summary>
    /// Digits and ordinal words from 1 to 10 map to the same ordinal number.
    /// </summary>
    private static readonly (string Token, int Ordinal)[] OrdinalSelectors =
    {
        ("1", 1), ("first", 1), ("2", 2), ("second", 2), ("3", 3), ("third", 3),
        ("4", 4), ("fourth", 4), ("5", 5), ("fifth", 5), ("6", 6), ("sixth", 6),
        ("7", 7), ("seventh", 7), ("8", 8), ("eighth", 8), ("9", 9), ("ninth", 9),
        ("10", 10), ("tenth", 10)
    };

    /// <summary>
    /// Front, left and right map to positions 0, 1 and 2, and each has a synonym.
    /// </summary>
    private static readonly (string Token, int Position)[] PositionSelectors =
    {
        ("front", 0), ("foremost", 0),
        ("left", 1), ("left-hand", 1),
        ("right", 2), ("right-hand", 2)
    };

    /// <summary>
    /// Matches exact text, or either string ending in the other as whole trailing words. "rusty
    /// key" matches "key", but "monkey" does not, because a space is required.
    /// </summary>
    internal static bool TargetMatchesCandidate(string candidate, string target) =>
        candidate.Equals(target, StringComparison.OrdinalIgnoreCase) ||
        candidate.EndsWith(" " + target, StringComparison.OrdinalIgnoreCase) ||
        target.EndsWith(" " + candidate, StringComparison.OrdinalIgnoreCase);

    internal static string NormalizeSearchIntent(string value)
    {
        // Trims, lower-cases and collapses runs of spaces, so "  Look   AROUND " becomes "look
        // around". Tabs are not split.
        var normalized = string.Join(' ',
            value.Trim().ToLowerInvariant()
                .Split(' ', StringSplitOptions.RemoveEmptyEntries));

        return normalized;
    }
    /// <summary>
    /// Only exact lower-case words match, so "Exit" fails unless it is normalized first.
    /// </summary>
    internal static bool IsLeaveLocationIntent(string value) =>
        value is "out" or "outside" or "leave" or "exit" or "escape";

    private sealed record EquippedItem(ItemDefinition Definition, bool IsWeapon, string Slot);
    /// <summary>
    /// Pairs a live monster with its definition and the spawn point it came from.
    /// </summary>
    private sealed record ActiveMonsterCombatant(
        MonsterInstance Instance, MonsterDefinition Definition, MonsterSpawnPoint SpawnPoint);
    private sealed record ActiveMonsterEncounter(IReadOnlyList<ActiveMonsterCombatant> Combatants);
    /// <summary>
    /// Holds a combatant's initiative together with a separate tie-breaker value.
    /// </summary>
    private sealed record CombatTurn(ActiveMonsterCombatant Combatant, int Initiative, int TieBreaker);
    private sealed record CurrencyDeposit(string DisplayName);
}
